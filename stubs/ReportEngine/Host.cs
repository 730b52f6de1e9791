// Stand-in for the host program's COM type that SystemInfoQueryOptions and
// SRS_Setup_ODBC_DataSource take as CCIObject. Nothing calls a member of it.
namespace sysproreportingservices
{
    public class sysproreportingservices
    {
    }
}

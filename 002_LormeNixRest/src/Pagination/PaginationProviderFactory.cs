/*
 * Chooses a pagination provider by exact match on the PaginationType connection value and builds
 * it from the same properties and table metadata.
 */
using LormeNix.Rest.DataContracts;
using LormeNix.Rest.Parser;

namespace LormeNix.Rest.Pagination
{
    public static class PaginationProviderFactory
    {
        public static PaginationProvider GetProvider(RestConnectionProperties properties, RestTableMetadata restTableMetadata)
        {
            PaginationProvider result = null;
            string paginationType = properties.GetConnectionValue("PaginationType");
            if (paginationType == "Offset")
            {
                result = new OffsetPaginationProvider(properties, restTableMetadata);
            }
            else if (paginationType == "NextToken")
            {
                result = new NextTokenPaginationProvider(properties, restTableMetadata);
            }
            else if (paginationType == "NextUrl")
            {
                result = new NextUrlPaginationProvider(properties, restTableMetadata);
            }
            else if (paginationType == "NextPage")
            {
                result = new NextPagePaginationProvider(properties, restTableMetadata);
            }
            // Any other value, including a missing or differently cased one, leaves the result
            // null.
            return result;
        }
    }
}

/*
 * Builds a relationship between two single-field keys; for example, ("Orders", "CustomerId",
 * "Customers", "Id") links Orders.CustomerId to Customers.Id.
 */
namespace LormeNix.Common.DataContracts
{
    public static class TableRelationshipInfoFactory
    {
        public static TableRelationshipInfo CreateSingleToSingle(string foreignKeyTableName, string foreignKeyFieldName,
                                                                 string targetTableName, string targetFieldName)
        {
            return new TableRelationshipInfo(new SingleKeyTableReference(foreignKeyTableName, foreignKeyFieldName),
                                new SingleKeyTableReference(targetTableName, targetFieldName));
        }
    }
}

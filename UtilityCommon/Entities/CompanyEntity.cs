/*
 * Holds a company's guidCompany, name and RFC as plain string properties.
 */
namespace UtilityCommon.Entities
{
    public class CompanyEntity
    {
        public string guidCompany { get; set; }
        public string name { get; set; }
        public string RFC { get; set; }
    }
}

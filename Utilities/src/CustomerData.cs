/*
 * Holds a customer's name, phone number, email and case ID as plain settable properties.
 */
namespace Utilities
{
    public class CustomerData
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string PhoneNumber { get; set; }
        public string EmailID { get; set; }
        public string CaseID { get; set; }
    }
}

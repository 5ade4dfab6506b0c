/*
 * Holds a user name and password that are set at construction and can't be changed from outside.
 */
namespace Utilities
{
    public class LoginInfo
    {
        public LoginInfo(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; private set; }

        public string Password { get; private set; }
    }
}

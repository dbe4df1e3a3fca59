// Stands in for the front's plugin SDK (written from the plugin's calls): users and credentials.
using System;

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
        Guid Id { get; }

        UserType Type { get; }

        bool IsSessionOpen { get; }
    }

    // What AuthenticateByPin returns; passed back to the operations that change data.
    public interface ICredentials
    {
    }

    public sealed class UserFullName
    {
        public UserFullName(string firstName, string lastName)
        {
            FirstName = firstName;
            LastName = lastName;
        }

        public string FirstName { get; }

        public string LastName { get; }
    }

    [Flags]
    public enum UserType
    {
        Waiter = 1
    }
}

// Stands in for the JalreZa framework's sign-in service, which is not rebuilt: accounts are kept
// in the configuration.
using System;
using System.Security.Principal;
using System.Threading.Tasks;

namespace JalreZa.Security
{
    public enum IdentityType
    {
        Credentials,
        PIN,
        EAN,
        KAS_BON,
        App_Manager,
        Mobi,
        Face_ID
    }

    public static class Principal
    {
        /// <summary>
        /// Succeeds when the configuration holds the key Account[identityType][idBranch][firstParam]
        /// with secondParam (empty for none) as its value; the user is then signed in.
        /// </summary>
        public static Task<bool> LoginAsync(IdentityType identityType, string firstParam, string secondParam, int idBranch)
        {
            string expected = ApplicationContext.ConfigurationManager.GetValue<string>($"Account[{identityType}][{idBranch}][{firstParam}]");
            bool succeeded = expected != null && expected == (secondParam ?? string.Empty);
            if (succeeded)
                ApplicationContext.User = new GenericPrincipal(new GenericIdentity(firstParam, identityType.ToString()), Array.Empty<string>());
            return Task.FromResult(succeeded);
        }
    }
}

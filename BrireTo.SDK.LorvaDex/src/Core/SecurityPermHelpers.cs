/*
 * Turns a numeric permission level into a bracketed, localized role label for display.
 */
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class SecurityPermHelpers
    {
        public static string GetSecurePermString(int permLevel)
        {
            var result = string.Empty;
            var userPermissions = (UserPermissions)permLevel;
            // Flags are tested from Super down to Guest and the first match wins, so a level
            // carrying both Admin and Guest shows the admin label; User, and a level with none of
            // these flags, give an empty string.
            if (userPermissions.HasFlag(UserPermissions.Super))
            {
                result = "(" + Resources.GIDS_super + ")";
            }
            else if (userPermissions.HasFlag(UserPermissions.Admin))
            {
                result = "(" + Resources.GIDS_admin + ")";
            }
            else if (userPermissions.HasFlag(UserPermissions.User))
            {
                result = string.Empty;
            }
            else if (userPermissions.HasFlag(UserPermissions.Guest))
            {
                result = "(" + Resources.GIDS_guest + ")";
            }
            else
            {
                result = string.Empty;
            }

            return result;
        }
    }
}

/*
 * Enumerates three install choices: none, all users, current user.
 */
namespace WelbeZo.Core
{
    public enum InstallMode
    {
        None,
        AllUsers,
        CurrentUser,
    }
}

/*
 * Saves credentials from an email and password, reads back a single UserPass, and clears all.
 */
namespace Phx42.Repositories
{
    public interface IUserPassRepository
    {
        void SaveUserPass(string email, string pass);
        Models.UserPass GetUserPass();

        void DeleteAll();
    }
}

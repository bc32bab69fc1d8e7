/*
 * Login request data: user name, password and client version.
 */
namespace Dravodor.VarastoStore.Model
{
    public class LoginDTO
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string ClientVer { get; set; }
    }

}

using System.Windows.Forms;

namespace FenriLix
{
    internal static class Gate
    {
        // The token the game is started with: the lowercase hex SHA-256 of the running launcher.
        public static string Token()
        {
            return Hash.File(Application.ExecutablePath);
        }
    }
}

/*
 * Named integer server code constants, with Success defined as 1.
 */
namespace MelraZo.Client
{
    public static class ServerCodes
    {
        public const int Success = 1;
        public const int NotLogin = -2;
        public const int PTPZSilverAlreadyClaimed = -7;
        public const int AuthenticationInvalid = 10005;
    }
}

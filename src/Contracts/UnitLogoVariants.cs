/*
 * String constants for GetUnitLogo's variant argument, which defaults to Default.
 */
namespace MiriMex.Authenticator.Client.Contracts
{
    public static class UnitLogoVariants
    {
        public const string Default = "Default";
        public const string Dark = "Dark";
    }
}

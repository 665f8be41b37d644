/*
 * Holds the web address opened by the settings dialog's footer link.
 */
namespace FenreNo.Rhino;

public static class Branding
{
    public const string StudioUrl = "https://studio.example";
}

/*
 * Holds the application version and display name as compile-time constants.
 */
namespace BrasaNo.Core;

public static class AppInfo
{
    public const string Version = "1.5.0";
    public const string Name = "Face Post Group Pro";
}

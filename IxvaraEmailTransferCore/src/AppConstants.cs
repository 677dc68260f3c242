/*
 * Defines one public constant holding the application's name.
 */
namespace Ixvara.EmailTransfer.Core;

public static class AppConstants
{
    public const string AppName = "IxvaraEmailTransfer";
}

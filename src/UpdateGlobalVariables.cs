/// <summary>
/// The launcher screen's state: the progress bar's amount (0 to 1), its text, and the last error.
/// </summary>
public static class UpdateGlobalVariables
{
    public static float amount;
    public static string text;
    public static string errorText;
    public static uint errorCode;
}

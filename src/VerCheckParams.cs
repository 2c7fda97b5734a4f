/// <summary>
/// Bundles three public string fields, a program name and two URLs, with no logic.
/// </summary>
class VerCheckParams {
    public string ProgName, URLversion, URLdownload;
}

/// <summary>
/// Holds three public string fields, Articlenumber, Revision and Path, with no behavior.
/// </summary>
public class imageinfo {
    public string Articlenumber, Revision, Path;
}

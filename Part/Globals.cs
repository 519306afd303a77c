/// <summary>
/// Holds a single shared LanroRo.LanroRoClass instance, created once by the static constructor.
/// </summary>
public static class Globals
{
    public static LanroRo.LanroRoClass pXLS;
    static Globals()
    {
        pXLS = new LanroRo.LanroRoClass();
    }
}

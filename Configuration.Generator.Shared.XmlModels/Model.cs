namespace Jalterex.WPF.Base
{
    /// <summary>
    /// Base class of the XML models. Nothing calls a member of it.
    /// </summary>
    public class Model
    {
    }
}

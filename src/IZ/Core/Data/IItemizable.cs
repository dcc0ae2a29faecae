namespace IZ.Core.Data
{
    /// <summary>Marks data that a dynamic page is built from.</summary>
    public interface IItemizable
    {
    }
}

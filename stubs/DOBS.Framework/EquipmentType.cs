// Stand-in replacing the maker's DOBS.Framework (own code written from its callers).
namespace DOBS.Framework
{
    /// <summary>The system types (Config SystemType).</summary>
    public enum EquipmentType
    {
        Main = 1,
        Review = 2,
    }
}

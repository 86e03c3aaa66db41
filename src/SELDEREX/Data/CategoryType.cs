/*
 * Scene categories, held in OMD's CategoryType field.
 */
namespace SELDEREX.Data
{
    public enum CategoryType
    {
        none,
        MetaMemory
    }
}

/*
 * Platform service contract that returns the name of the default font family.
 */
namespace DoDaWord.Common
{
    public interface IDefaultFont
    {
        string GetDefaultFontFamily();
    }
}

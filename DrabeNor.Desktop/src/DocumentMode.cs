/*
 * Lists the three modes a document can be in: reading, editing or comparing.
 */
namespace DrabeNor.Desktop;

public enum DocumentMode
{
    Reading,
    Editing,
    Comparing
}

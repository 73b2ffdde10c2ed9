// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
namespace GUIFramework
{
    /// <summary>The game's text input field (a TextMeshPro input field).</summary>
    public partial class GuiInputField : TMPro.TMP_InputField
    {
    }
}

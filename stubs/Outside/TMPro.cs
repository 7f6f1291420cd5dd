// Stand-in for TextMeshPro (not its code): the text and dropdown state the game reads and sets.
using UnityEngine.UI;

namespace TMPro
{
    public class TextMeshProUGUI : Graphic
    {
        public string text { get; set; } = "";
    }

    public class TMP_Dropdown : Selectable
    {
        public int value { get; set; }
    }
}

// Stand-in for TextMeshPro: texts whose Rebuild throws when their font is missing, as a text whose
// font no longer loads.
using System;
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
    }

    public class TMP_Text : MonoBehaviour
    {
        public TMP_FontAsset font;
        public int rebuildCount;

        protected void RebuildText()
        {
            if (font == null)
            {
                throw new NullReferenceException($"{name} has no font.");
            }
            rebuildCount++;
        }
    }

    public class TextMeshPro : TMP_Text
    {
        public void Rebuild() => RebuildText();
    }

    public class TextMeshProUGUI : TMP_Text
    {
        public void Rebuild() => RebuildText();
    }
}

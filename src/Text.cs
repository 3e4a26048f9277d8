/*
 * Serializable shapes for a versioned text document holding tokens, labels and English and Russian
 * strings.
 */
using System;
using BepInEx.Logging;
using UnityEngine;

namespace MonsterMetamorphosis
{
    [Serializable]
    public class ModText { public string token; public string label; public string en; public string ru; }
    [Serializable]
    public class TextDocument { public int schemaVersion = 1; public ModText[] texts = new ModText[0]; }
}

/*
 * Serializable record of one scene: its name, type and expansion.
 */
using System;

namespace MonsterMetamorphosis
{
    [Serializable]
    public class SceneCatalogRow
    {
        public string scene;
        public string name;
        public string type;
        public string expansion;
    }
}

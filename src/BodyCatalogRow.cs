/*
 * Serializable record of one body: its name, a reason, and role flags.
 */
using System;

namespace MonsterMetamorphosis
{
    [Serializable]
    public class BodyCatalogRow
    {
        public string body;
        public string name;
        public string reason;
        public bool playable;
        public bool storyBoss;
        public bool survivor;
    }
}

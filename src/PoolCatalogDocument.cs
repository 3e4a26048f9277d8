/*
 * Serializable catalog document holding game info, bodies, scenes, cards and warnings, with a
 * schema version.
 */
using System;

namespace MonsterMetamorphosis
{
    [Serializable]
    public class PoolCatalogDocument
    {
        public string game;
        public string exportedUtc;
        public BodyCatalogRow[] bodies;
        public SceneCatalogRow[] scenes;
        public PoolCatalogRow[] cards;
        public string[] warnings;
        /// <summary>
        /// Defaults to 1 when not set otherwise.
        /// </summary>
        public int schemaVersion = 1;
    }
}

/*
 * Serializable record of one pool card: where it comes from, its body and name, its unlock
 * conditions, its weights at pool, entry, category and card level, its minimum stage, its cost,
 * and its flags.
 */
using System;

namespace MonsterMetamorphosis
{
    [Serializable]
    public class PoolCatalogRow
    {
        public string pool;
        public string asset;
        public string entry;
        public string condition;
        public string category;
        public string body;
        public string name;
        public string reason;
        public string requiredUnlock;
        public string forbiddenUnlock;
        /// <summary>
        /// The four weights are stored separately, one for each level of nesting.
        /// </summary>
        public float poolWeight;
        public float entryWeight;
        public float categoryWeight;
        public float cardWeight;
        public int minStage;
        public int cost;
        public bool playable;
        public bool storyBoss;
    }
}

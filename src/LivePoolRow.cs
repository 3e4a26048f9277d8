/*
 * Serializable records of one scene's live pool, with its stage number and export time, and each
 * weighted form in it.
 */
using System;

namespace MonsterMetamorphosis
{
    [Serializable]
    public class LivePoolRow
    {
        public string scene;
        public string name;
        public string exportedUtc;
        public int stage;
        public LiveFormRow[] forms;
    }

    [Serializable]
    public class LiveFormRow
    {
        public string body;
        public string name;
        /// <summary>
        /// Relative weight of this form within its pool.
        /// </summary>
        public float weight;
    }
}

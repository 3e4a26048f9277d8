/*
 * Serializable wrapper that holds an array of live pool rows.
 */
using System;

namespace MonsterMetamorphosis
{
    [Serializable]
    public class LivePoolDocument
    {
        public LivePoolRow[] pools;
    }
}

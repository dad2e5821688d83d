/*
 * Holds a thread's name and a working flag, both set together by the constructor.
 */
using System;

namespace WBFSSync
{
    struct THREADINFO
    {
        public string Name;
        public bool Working;

        public THREADINFO(String name, bool working)
        {
            Name = name;
            Working = working;
        }
    }
}

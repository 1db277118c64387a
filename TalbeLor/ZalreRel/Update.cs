/*
 * Holds the server's JSON reply: the available version and its download link.
 */
using System;

namespace ZalreRel {
    class Update {
        public int version{ get; set; }
        public Uri link{ get; set; }
    }
}

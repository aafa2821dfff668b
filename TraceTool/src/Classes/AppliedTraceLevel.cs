/*
 * Records one applied trace-level file: its name, its source file, when the record was made (local
 * time), and whether it was added or set.
 */
using System;

namespace TraceTool.Classes
{
    public class AppliedTraceLevel
    {
        public enum Applied
        {
            Add,
            Set
        }

        /// <summary>
        /// The constructor leaves this unset, so it holds Add, the enum's zero member, unless a
        /// caller assigns Set.
        /// </summary>
        public Applied applied;
        public DateTime date;
        public string file = "";
        public string name = "";

        public AppliedTraceLevel(string name, string file)
        {
            this.name = name;
            this.file = file;
            date = DateTime.Now;
        }
    }
}

/*
 * Group type record with two built-in type names, kept both as a constant JSON array of name
 * objects and as a static list in the same order.
 */
using System;
using System.Collections.Generic;

namespace Administration.Data.Models.Structure {
    public class GroupType : DefaultObject {
        public const string Group = "Group";
        public const string Cohort = "Cohort";
        public const string DefaultJson = @"[{""name"":""Group""},{""name"":""Cohort""}]";

        public Guid GroupTypeId { get; set; }
        public bool SystemDefault { get; set; } = false;
        public bool? IsInUse { get; set; } = null;

        public static List<string> Default = new List<string>()
        {
            Group,
            Cohort
        };

    }
}

/*
 * Plain data holder for a model element to synchronise: its identity and metadata, its tagged
 * values, and which attributes and tag values act as matching keys. Name and Alias are marked as
 * keys through their paired bool and operator properties. Nothing in this class keeps TagValuesKey
 * and TagValuesKeyOperator in step.
 */
using SyncExcel.Core;
using System;
using System.Collections.Generic;

namespace SyncExcel.Model
{
    public class Element
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Stereotype { get; set; }
        public string Author { get; set; }
        public string PackageGUID { get; set; }
        public string GUID { get; set; }
        public string Notes { get; set; }
        public string Alias { get; set; }
        public string Version { get; set; }
        public string Status { get; set; }
        public string Phase { get; set; }
        public string Keywords { get; set; }
        public List<string> PackageURL { get; set; }
        public List<string> AttributesToSync { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public List<TagValue> TagValues { get; set; }
        public List<string> TagValuesKey { get; set; }
        public List<string> TagValuesKeyOperator { get; set; }
        public bool AliasIsKey { get; set; }
        public string AliasKeyOperator { get; set; }
        public bool NameIsKey { get; set; }
        public string NameKeyOperator { get; set; }
    }
}

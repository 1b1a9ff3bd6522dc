using System.Collections.Generic;
using System.Linq;

namespace DRABEBEX
{
    /// <summary>Rules and nested sets joined by AND or OR.</summary>
    internal class SfSet
    {
        public bool IsAnd = true;
        public List<SfRule> Rules = new List<SfRule>();
        public List<SfSet> Sets = new List<SfSet>();

        /// <summary>True when no rule here or below names a parameter.</summary>
        public bool IsEmptyDeep() => Rules.All(r => string.IsNullOrWhiteSpace(r.ParamName)) && Sets.All(s => s.IsEmptyDeep());
    }
}

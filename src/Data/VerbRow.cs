/*
 * Data row holding one verb's forms: imperative, past, present, plural past and plural present,
 * plus a Code string and an Id. The parameterless constructor leaves every property at its default
 * so it can be filled one property at a time, while the other constructor sets all seven values.
 */
using System;

namespace Pulse.Data
{
    public class VerbRow
    {
        public Guid Id
        {
            get;
            set;
        }

        public string ImperativeTense
        {
            get;
            set;
        }

        public string PastTense
        {
            get;
            set;
        }

        public string PresentTense
        {
            get;
            set;
        }

        public string PluralPastTense
        {
            get;
            set;
        }

        public string PluralPresentTense
        {
            get;
            set;
        }

        public string Code
        {
            get;
            set;
        }

        public VerbRow()
        { }

        /// <summary>
        /// The six string arguments are positional, so two swapped tense arguments compile
        /// silently; check the order against the parameter list.
        /// </summary>
        public VerbRow(Guid id, string imperativeTense, string pastTense, string presentTense, string pluralPastTense, string pluralPresentTense, string code)
        {
            this.Id = id;
            this.ImperativeTense = imperativeTense;
            this.PastTense = pastTense;
            this.PresentTense = presentTense;
            this.PluralPastTense = pluralPastTense;
            this.PluralPresentTense = pluralPresentTense;
            this.Code = code;
        }
    }
}

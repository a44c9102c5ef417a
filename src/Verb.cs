/*
 * Holds a verb's id, its code and its imperative, past, present and plural tense forms, and maps a
 * stored VerbRow onto that shape.
 */
using System;
using Pulse.Data;

namespace Pulse
{
    public class Verb
    {
        public Guid Id { get; set; }
        public string ImperativeTense { get; set; }
        public string PastTense { get; set; }
        public string PresentTense { get; set; }
        public string PluralPastTense { get; set; }
        public string PluralPresentTense { get; set; }
        /// <summary>
        /// VerbActivity passes Code to its base class as the activity type.
        /// </summary>
        public string Code { get; set; }

        public Verb()
        {

        }

        public Verb(Guid id, string imperativeTense, string pastTense, string presentTense, string pluralPastTense, string pluralPresentTense, string code)
        {
            Id = id;
            ImperativeTense = imperativeTense;
            PastTense = pastTense;
            PresentTense = presentTense;
            PluralPastTense = pluralPastTense;
            PluralPresentTense = pluralPresentTense;
            Code = code;
        }

        /// <summary>
        /// Returns null for a null row instead of throwing, so a caller must check the result
        /// before using it as a VerbActivity verb, whose Code is read at once.
        /// </summary>
        internal static Verb CreateFrom(VerbRow verbRow)
        {
            if (verbRow == null)
                return null;
            return new Verb(
                verbRow.Id,
                verbRow.ImperativeTense,
                verbRow.PastTense,
                verbRow.PresentTense,
                verbRow.PluralPastTense,
                verbRow.PluralPresentTense,
                verbRow.Code
                );
        }
    }
}

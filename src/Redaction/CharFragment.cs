using System;
using System.Collections.Generic;
using WebSupergoo.ABCpdf12.Operations;

namespace PelleRo.Redaction
{
    /// <summary>
    /// One character of a page's text: the fragments that drew it, whether it belongs to a found
    /// command (Found) and whether it is part of a recorded field (Field).
    /// </summary>
    public struct CharFragment
    {
        public Boolean Found;
        public Boolean Field;
        public List<TextFragment> fragments;
    }
}

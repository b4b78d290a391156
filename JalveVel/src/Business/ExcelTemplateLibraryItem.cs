/*
 * A plain settable record for one entry of an Excel template library: its file, display name,
 * icon, help links and flags for being a category, a system template, a favorite, runnable, using
 * a symbol list or declaring lookahead. It holds no logic, and every property is an auto-property
 * that starts at null or false.
 */
using System;
using System.Drawing;
using System.Reflection;

namespace JalveVel.Business
{
    internal class ExcelTemplateLibraryItem
    {
        [Obfuscation(Exclude = true)]
        public String Filename { get; set; }
        [Obfuscation(Exclude = true)]
        public String Name { get; set; }
        [Obfuscation(Exclude = true)]
        public Boolean UsesSymbolList { get; set; }
        [Obfuscation(Exclude = true)]
        public Boolean CanRun { get; set; }
        [Obfuscation(Exclude = true)]
        public Boolean IsCategory { get; set; }
        [Obfuscation(Exclude = true)]
        public Boolean IsSystemTemplate { get; set; }
        [Obfuscation(Exclude = true)]
        public Image Icon { get; set; }
        [Obfuscation(Exclude = true)]
        public String HelpVideoUrl { get; set; }
        [Obfuscation(Exclude = true)]
        public String HelpPageUrl { get; set; }
        [Obfuscation(Exclude = true)]
        public Boolean IsFavorite { get; set; }
        [Obfuscation(Exclude = true)]
        public Boolean DeclaresLookahead { get; set; }
    }
}

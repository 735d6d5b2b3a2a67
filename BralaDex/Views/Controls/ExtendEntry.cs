/*
 * Entry subclass that rewrites or rejects each text edit as it happens. When Uppercase is on,
 * typed text is upper-cased. When AllowedChars is non-empty, an edit containing any other
 * character is undone as a whole.
 */
using System;
using Xamarin.Forms;

namespace BralaDex.Views.Controls
{
	public class ExtendEntry : Entry
	{
        public static readonly BindableProperty UppercaseProperty = BindableProperty.Create("Uppercase", typeof(bool), typeof(ExtendEntry), false);

        public bool Uppercase
        {
            get { return (bool)GetValue(UppercaseProperty); }
            set { SetValue(UppercaseProperty, value); }
        }

        public static readonly BindableProperty AllowedCharsProperty = BindableProperty.Create("AllowedChars", typeof(string), typeof(ExtendEntry));

        public string AllowedChars
        {
            get { return (string)GetValue(AllowedCharsProperty); }
            set { SetValue(AllowedCharsProperty, value); }
        }

        public ExtendEntry() : base()
        {
            // The handler is attached once per instance, so the filter runs for every change,
            // including text set in code or through a binding.
            TextChanged += ExtendEntry_TextChanged;
        }

        void ExtendEntry_TextChanged(object p_objSender, TextChangedEventArgs p_tceaArgs)
        {
            if (p_tceaArgs.NewTextValue == null)
                return;

            string strNewTextValueAdjust = p_tceaArgs.NewTextValue;

            // Upper-casing runs before the character check, so with Uppercase on, AllowedChars
            // must list the capital forms: "AB" accepts a typed "a" because it becomes "A".
            if (Uppercase)
            {
                strNewTextValueAdjust = strNewTextValueAdjust.ToUpper();
            }
            if (!String.IsNullOrEmpty(AllowedChars))
            {
                foreach (char c in strNewTextValueAdjust)
                {
                    if (AllowedChars.IndexOf(c) < 0)
                    {
                        // One bad character rejects the whole edit, not just that character:
                        // pasting "A1" into "B" with AllowedChars "AB" leaves "B".
                        strNewTextValueAdjust = p_tceaArgs.OldTextValue;
                        break;
                    }
                }
            }

            // Assigning Text raises TextChanged again, but that pass finds nothing to change, so
            // the recursion stops after one extra call.
            if (p_tceaArgs.NewTextValue != strNewTextValueAdjust)
            {
                ((Entry)p_objSender).Text = strNewTextValueAdjust;
            }
        }

	}
}

/*
 * Style resource class whose static constructor refreshes Android resource ID values before the
 * class is first used.
 */
using Android.Runtime;

namespace BralaDex.Droid
{
    public partial class Resource
    {
        public partial class Style
        {
            static Style()
            {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }

            /// <summary>
            /// The private constructor stops code outside the class from creating instances.
            /// </summary>
            private Style()
            {
            }
        }
    }
}

/*
 * Contract for objects that accept one parameter of any type.
 */
namespace BralaDex.ViewModels
{
    public interface IParameter
    {
        void SetParameter( object parameter );
    }
}

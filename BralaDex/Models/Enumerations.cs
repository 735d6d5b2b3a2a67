/*
 * Enumerations whose last member, Count, equals the number of values before it.
 */
namespace BralaDex.Models
{
    enum TagTypes
    {
        Numeric,
        Alphanumeric,
        Count
    }

    enum Rains
    {
        None,
        Soft,
        Strong,
        Count
    }

    enum StructuralTypes
    {
        Pole,
        CrossBeam,
        Count
    }
}

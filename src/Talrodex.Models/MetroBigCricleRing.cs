/*
 * Declares an empty model class that has no fields or methods.
 */
namespace Talrodex.Models
{
    class MetroBigCricleRing
    {
    }
}

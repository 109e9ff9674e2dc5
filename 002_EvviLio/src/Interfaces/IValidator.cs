/*
 * Checks one string and returns true when it is accepted.
 */
namespace EvviLio.Interfaces
{
    public interface IValidator
    {
        bool IsValid(string text);
    }
}

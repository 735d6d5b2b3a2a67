/*
 * Enumerates activation states: not loaded, pending, succeeded, or one of several failure reasons.
 */
namespace WELRINEX.SoftwareLock
{
	public enum ActivationStatus { NotLoaded, Pending, Succeed, NoCode, InvalidFormat, InvalidCode, DeadlineReached }
}

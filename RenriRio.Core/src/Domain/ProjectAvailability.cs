/*
 * Available is 0, so an unset availability reads as Available.
 */
namespace RenriRio.Core.Domain;

public enum ProjectAvailability { Available, Missing, Inaccessible }

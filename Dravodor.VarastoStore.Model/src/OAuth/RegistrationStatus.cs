/*
 * Client registration states; Invalid is negative and zero is unnamed.
 */
namespace Dravodor.VarastoStore.Model.OAuth;

public enum RegistrationStatus
{
    Invalid = -1,
    
    New = 1,
    Pending = 2,
    Approved = 3,
    Disapproved = 4,
    
    None = 5
}

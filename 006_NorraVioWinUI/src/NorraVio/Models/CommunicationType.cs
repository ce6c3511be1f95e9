/*
 * Has no named members, so an unset value is 0, and no member carries that name.
 */
namespace NorraVio.Models;

public enum CommunicationType
{
}

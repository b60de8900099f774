/*
 * Empty class in the contracts namespace with no members.
 */
namespace Administration.Data.Contracts
{
    public class ISqlAuthenticationProvider
    {
    }
}

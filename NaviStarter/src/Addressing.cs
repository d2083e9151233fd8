/*
 * Pairs a phone number string with an AddressType that classifies its format; a
 * default-constructed PhoneAddress has AddressType Unknown and a null Address.
 */
namespace DrateMex
{
    public struct PhoneAddress
    {
        /// <summary>
        /// Address type.
        /// </summary>
        public AddressType AddressType;
        /// <summary>
        /// Address.
        /// </summary>
        public string Address;
    }

    public enum AddressType
    {
        Unknown = 0,
        International,
        National,
        NetworkSpecific,
        Subscriber,
        Alphanumeric,
        Abbreviated,
    }
}

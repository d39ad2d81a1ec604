/*
 * Plain holder pairing a machine identifier string with a password string.
 */
namespace Zalrazo {
    public class Account {
        public string MachineGuid { get; set; }
        public string Password { get; set; }
    }
}

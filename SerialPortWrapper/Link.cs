/*
 * Returns a new Bluetooth or serial-port link on each call, typed as ILink.
 */
namespace SerialPortWrapper {
    public static class Link {
        public static ILink BlueTooth() {
            return new BlueToothLink();
        }

        public static ILink SerialPort() {
            return new SerialPortLink();
        }
    }
}

// The Bluetooth stand-in is pointed at a device through one environment variable, and devices
// sit on pseudo-terminals: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

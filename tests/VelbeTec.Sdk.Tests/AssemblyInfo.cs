// The SDK keeps process-wide state (Platform, RoomLoad, RoomPresence, the ghost pool), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

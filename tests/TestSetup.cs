using Xunit;

// The tests share the studio's data folder (config, device key, chats), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

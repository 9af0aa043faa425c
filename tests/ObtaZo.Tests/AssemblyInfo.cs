using Xunit;

// The services keep static state (configuration, language, wallet.dat beside the test executable).
[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly)]

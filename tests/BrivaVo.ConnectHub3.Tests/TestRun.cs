/*
 * Runs the tests one at a time: DIContainer is static and the printer stand-in holds fixed ports,
 * so the whole run shares one app (AppHost).
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

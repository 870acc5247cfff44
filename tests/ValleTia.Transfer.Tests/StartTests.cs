/*
 * Checks that AddinMain ends by throwing the licence refusal, yet still leaves
 * TransferCommands.GoOfflineToStation set. The assembly attribute turns off parallel test runs for
 * the whole test assembly.
 */
using System;
using ValleTia.Transfer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValleTia.Transfer.Tests
{
    public class StartTests
    {
        [Fact]
        public void AddinMainEndsInTheLicenceRefusal()
        {
            var ex = Assert.Throws<InvalidOperationException>(() => TransferAddin.AddinMain());
            Assert.Contains("No licence is available", ex.Message);
            Assert.NotNull(TransferCommands.GoOfflineToStation);
        }
    }
}

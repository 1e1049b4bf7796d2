using Cysator.Licensing;

namespace Cysator.Tests.Licensing;

public class LicenseCacheStoreTests
{
    [Fact]
    public void Store_keeps_what_it_saved_and_clear_keeps_only_the_clock()
    {
        var dir = Path.Combine(Path.GetTempPath(), "cysator-lic-cache-" + Guid.NewGuid().ToString("N"));
        try
        {
            var seen = new DateTimeOffset(2026, 10, 29, 12, 0, 0, TimeSpan.Zero);
            var store = new LicenseCacheStore(dir);
            store.Save(new LicenseCacheRecord
            {
                Token = "t", LastSeenUtc = seen, Email = "a@b.pl",
                AccessToken = "acc", RefreshToken = "ref", AccessExpiresAt = seen.AddHours(1),
            });

            var loaded = new LicenseCacheStore(dir).Load();
            Assert.Equal(("t", seen, "a@b.pl", "acc", "ref", seen.AddHours(1)),
                (loaded.Token, loaded.LastSeenUtc, loaded.Email, loaded.AccessToken, loaded.RefreshToken, loaded.AccessExpiresAt));

            store.ClearTokensKeepingClock(seen.AddDays(1));
            var cleared = store.Load();
            Assert.Equal((null, seen.AddDays(1), null, null, null, null),
                (cleared.Token, cleared.LastSeenUtc, cleared.Email, cleared.AccessToken, cleared.RefreshToken, cleared.AccessExpiresAt));
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
    }
}

/*
 * Tests the game-session storage plug-in on in-memory key-value storage, and the security-profile
 * provider on an application context that holds a session. A stored session must read back field
 * by field, keeping its full-tick creation time even under a local offset with minutes. Ending a
 * session removes only unfrozen ones until everything is erased. The profile comes from the
 * current session's metadata, or the provider throws MissingGameSessionException. xUnit builds a
 * new instance for each test, so every test starts with empty storage and a context with no
 * session.
 */
using System;
using System.Collections.Generic;
using Amazon.Fuel.Common.Contracts;
using Amazon.Fuel.Plugin.GameSessionStorage;
using Stubs;
using Xunit;

namespace Tests {
    public class GameSessionStorageTests {
        private readonly InMemoryKeyValStorage _secureStorage = new InMemoryKeyValStorage();
        private readonly ApplicationContext _context = new ApplicationContext();

        /// <summary>
        /// Created carries 1234567 extra ticks past 18:30:00 UTC, so the round trip must keep all
        /// seven sub-second digits.
        /// </summary>
        private static GameSession Session(bool frozen, Dictionary<string, string> metadata) {
            return new GameSession {
                Created = new DateTime(2026, 12, 1, 18, 30, 0, DateTimeKind.Utc).AddTicks(1234567),
                EntitlementId = "ent", ProductId = "prod", ProductTitle = "title", ProductVersionId = "ver",
                ProductVersionName = "1.0", ProductSku = "sku", GameMetadata = metadata, Frozen = frozen,
                UserDisplayName = "player", SdkLocale = "en-US"
            };
        }

        [Fact]
        public void StoredSessionReadsBackEqual() {
            var storage = new GameSessionStorage(_secureStorage);
            var session = Session(true, new Dictionary<string, string> {{"a", "1"}, {"b", "2"}});

            storage.SetGameSession("s1", session);
            var read = storage.GetGameSession("s1");

            // Each field is kept under STORAGE_CONTEXT with the key "<id>.<field>", so the
            // ProductId of session s1 is stored at "s1.productId".
            Assert.Equal("prod", _secureStorage.Get(GameSessionStorage.STORAGE_CONTEXT, "s1.productId"));
            // Created is compared after ToUniversalTime because the value read back may come in
            // local time.
            Assert.Equal(session.Created, read.Created.ToUniversalTime());
            Assert.Equal(session.GameMetadata, read.GameMetadata);
            Assert.True(read.Frozen);
            Assert.Equivalent(new {session.EntitlementId, session.ProductId, session.ProductTitle,
                session.ProductVersionId, session.ProductVersionName, session.ProductSku,
                session.UserDisplayName, session.SdkLocale}, read);
            Assert.Null(storage.GetGameSession("unknown"));

            // In a local offset with minutes (+05:30) the date keeps them, and one stored before
            // with the offset's hours alone still reads.
            var tz = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Kolkata");
            TimeZoneInfo.ClearCachedData();
            try {
                storage.SetGameSession("s2", session);
                Assert.Equal(session.Created, storage.GetGameSession("s2").Created.ToUniversalTime());
                // Writing "s2.date" straight into the backing store replaces only the date and
                // keeps the other s2 fields written by SetGameSession. "+00" is the hours-only
                // offset form.
                _secureStorage.Put(GameSessionStorage.STORAGE_CONTEXT,
                    new KeyValStorageItem("s2.date", "2026/12/01 18:30:00.1234567+00"));
                Assert.Equal(session.Created, storage.GetGameSession("s2").Created.ToUniversalTime());
            } finally {
                // TZ is restored, possibly to null, which removes the variable, and the cache is
                // cleared again. This keeps the Kolkata zone from leaking into other tests even
                // when an assert fails.
                Environment.SetEnvironmentVariable("TZ", tz);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void EndSessionKeepsFrozenUntilEraseAll() {
            var storage = new GameSessionStorage(_secureStorage);
            storage.SetGameSession("open", Session(false, null));
            storage.SetGameSession("frozen", Session(true, null));

            storage.EndSession("open");
            storage.EndSession("frozen");
            Assert.Null(storage.GetGameSession("open"));
            Assert.NotNull(storage.GetGameSession("frozen"));

            storage.EraseAllSessions();
            Assert.Null(storage.GetGameSession("frozen"));
        }

        [Fact]
        public void SecurityProfileComesFromCurrentSession() {
            var provider = new SecurityProfileIdProvider(_context);
            // With no "Amazon_scopes" entry, the single scope is the profile id plus ":user_id",
            // so "profile" gives "profile:user_id".
            var metadata = new Dictionary<string, string> {{"Amazon_securityProfileId", "profile"}};
            _context.GameSession = Session(false, metadata);

            var profile = provider.GetSecurityProfile();
            Assert.Equal("profile", profile.SecurityProfileId);
            Assert.Equal(new[] {"profile:user_id"}, profile.Scopes);

            // This is the same dictionary the context's session holds, so the added "a,b" shows up
            // on the next call, split at the comma.
            metadata["Amazon_scopes"] = "a,b";
            Assert.Equal(new[] {"a", "b"}, provider.GetSecurityProfile().Scopes);
        }

        [Fact]
        public void SecurityProfileNeedsSessionWithProfileId() {
            var provider = new SecurityProfileIdProvider(_context);
            Assert.Throws<MissingGameSessionException>(() => provider.GetSecurityProfile());

            _context.GameSession = Session(false, new Dictionary<string, string>());
            Assert.Throws<MissingGameSessionException>(() => provider.GetSecurityProfile());

            _context.GameSession = Session(false, null);
            Assert.Throws<MissingGameSessionException>(() => provider.GetSecurityProfile());
        }
    }
}

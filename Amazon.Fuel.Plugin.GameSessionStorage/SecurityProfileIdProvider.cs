/*
 * Builds the security profile id and scope list for the current game session from that session's
 * metadata, which is read from the application context on each call.
 */
using Amazon.Fuel.Common.Contracts;
using Amazon.Fuel.Common.Logging;

namespace Amazon.Fuel.Plugin.GameSessionStorage {
    public class SecurityProfileIdProvider : ISecurityProfileProvider {
        private readonly IApplicationContext _applicationContext;

        public SecurityProfileIdProvider(IApplicationContext applicationContext) {
            _applicationContext = applicationContext;
        }

        /// <summary>
        /// Throws MissingGameSessionException when there is no current session or its metadata
        /// is null or lacks a security profile id.
        /// </summary>
        public SecurityProfileData GetSecurityProfile() {
            var gameSession = _applicationContext.GameSession;
            if(gameSession?.GameMetadata == null || !gameSession.GameMetadata.ContainsKey("Amazon_securityProfileId")) {
                var errorMsg = $"No Game Session available. ProductId: {gameSession?.ProductId}";
                FuelLog.Warn(errorMsg);
                throw new MissingGameSessionException(errorMsg);
            }
            var securityProfileId = gameSession.GameMetadata["Amazon_securityProfileId"];
            // Default scope list, used when the metadata has no scopes entry.
            var scopes = new[] {"profile:user_id"};
            if(gameSession.GameMetadata.ContainsKey("Amazon_scopes")) {
                // Splits on commas only: "a, b" yields "a" and " b" with its leading space, and an
                // empty value yields one empty scope.
                scopes = gameSession.GameMetadata["Amazon_scopes"].Split(',');
            }
            return new SecurityProfileData {SecurityProfileId = securityProfileId, Scopes = scopes};
        }
    }
}

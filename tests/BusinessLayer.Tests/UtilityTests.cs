using System.Net.Http;
using DataLayer.EmailConfigurations;
using DataLayer.Utils.ObjectStorage;
using DataLayer.Utils.TokenClaims;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BusinessLayer.Tests
{
    [Collection("app")]
    public class UtilityTests
    {
        private readonly AppFixture _app;
        public UtilityTests(AppFixture app) => _app = app;

        [Fact]
        public async Task StoredObjectComesBackThroughPresignedUrl()
        {
            var storage = _app.App.Services.GetRequiredService<IObjectStorageService>();
            var bytes = new byte[] { 1, 2, 3, 250, 0, 7 };
            var result = await storage.CreateObject("utility", AppFixture.FormFile(bytes, "blob.bin"), "blob.bin");
            Assert.Equal(200, (int)result.StatusCode);
            var url = await storage.GetObject("utility/blob.bin", 5);
            Assert.StartsWith("http://", url);
            Assert.Equal(bytes, await new HttpClient().GetByteArrayAsync(url));
        }

        [Fact]
        public async Task EmailReachesSmtpServer()
        {
            using var scope = _app.NewScope();
            var sent = await scope.ServiceProvider.GetRequiredService<IEmailServices>()
                .SendEmailAsync("someone@prms.test", "Utility check 4711", "<p>hello</p>");
            Assert.True(sent);
            await _app.WaitForMail("Utility check 4711");
        }

        [Fact]
        public async Task TokenCarriesTheUserId()
        {
            var user = await _app.CreateUserAsync($"token-{Guid.NewGuid():N}@prms.test", "Secret1!");
            using var scope = _app.NewScope();
            _app.SignIn(scope.ServiceProvider, user);
            Assert.Equal(user.Id, scope.ServiceProvider.GetRequiredService<IJwtToken>().ExtractUserId());
        }
    }
}

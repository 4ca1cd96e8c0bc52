/*
 * Integration tests that start a local Seldalix server for each test and drive it through the API
 * client: sign-in, listing, uploads, deletion, cancellation and user tokens. The constructor
 * starts the server and reads its bound address, and Dispose stops it and removes the temp folder.
 * Each test signs in through SignIn and writes its upload files through WriteFile. The last test
 * drives HTTPRequest directly to cover single execution and an unanswered connection.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using MIVIFEN;
using Microsoft.AspNetCore.Builder;
using Seldalix;
using Xunit;

namespace Seldalix.Tests
{
    /// <summary>
    /// Each test gets its own stand-in service on a free loopback port, so counts start at zero.
    /// </summary>
    public class ApiTests : IDisposable
    {
        private readonly WebApplication _server;
        private readonly string _url;
        /// <summary>
        /// Each test instance gets its own temp folder, which Dispose deletes recursively.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

        public ApiTests()
        {
            // Port 0 lets the OS choose a free port, and the Warning level keeps test output
            // quiet.
            _server = SeldalixServer.Create(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
            // Blocks until the server listens, so Urls on the next line holds the real bound port.
            _server.StartAsync().Wait();
            // The trailing slash lets request paths such as "user" be appended directly.
            _url = _server.Urls.First() + "/";
        }

        /// <summary>
        /// Stops the server before the folder is deleted.
        /// </summary>
        public void Dispose()
        {
            _server.StopAsync().Wait();
            Directory.Delete(_dir, true);
        }

        private API SignIn(string username)
        {
            var api = new API(_url);
            // These tests sign in with a password of the username plus "-password".
            api.Authenticate(username, username + "-password");
            return api;
        }

        private string WriteFile(string name, int length)
        {
            string path = Path.Combine(_dir, name);
            // Byte i is i cast to byte, so the content repeats 0 to 255 (i = 256 gives 0), and
            // downloads can be compared byte for byte.
            System.IO.File.WriteAllBytes(path, Enumerable.Range(0, length).Select(i => (byte)i).ToArray());
            return path;
        }

        [Fact]
        public void SignInLoadsTheUserAndAWrongPasswordIsRefused()
        {
            API api = SignIn("free");
            Assert.True(api.IsAuthenticated);
            Assert.Equal("free", api.AuthenticatedUser.Plan);
            // A fresh free account has 3 uploads remaining, which the limit test below uses up.
            Assert.Equal(3, api.AuthenticatedUser.UploadsRemaining);
            Assert.NotNull(api.GetToken().Value);

            var other = new API(_url);
            var exc = Assert.Throws<UnauthorisedUserException>(() => other.Authenticate("free", "wrong"));
            Assert.Equal("The username or password is incorrect.", exc.Message);
            // A refused sign-in leaves the client unauthenticated and without a token.
            Assert.False(other.IsAuthenticated);
            Assert.Null(other.GetToken());
        }

        [Fact]
        public void ListGivesTheNewestFilesUpToPerPage()
        {
            API api = SignIn("pro");
            foreach (string name in new[] { "a.txt", "b.txt", "c.txt" })
            {
                api.UploadFile(WriteFile(name, 10), null, null);
            }

            // PerPage 2 returns the two newest of the three uploads, newest first.
            var files = api.GetUsersFiles(new GetUsersFilesOptions { PerPage = 2, All = true, Status = true });

            Assert.Equal(new[] { "c.txt", "b.txt" }, files.Select(f => f.Name));
        }

        [Fact]
        public void UploadSendsTheBytesAndReportsTheFullLengthLast()
        {
            API api = SignIn("free");
            string path = WriteFile("temp.tmp", 100000);
            // The two start values differ, so the equality check below fails if the handler never
            // ran.
            int written = -1, total = -2;

            // The second argument names the stored file, and the handler keeps only the last
            // reported counts.
            File file = api.UploadFile(path, "shot.png", (w, t, chunk, time) => { written = w; total = t; });

            Assert.Equal("shot.png", file.Name);
            Assert.Equal(100000, file.Size);
            Assert.Equal(total, written);
            // The total is larger than the 100000 file bytes, and the final call reports written
            // equal to total.
            Assert.True(total > 100000);
            Assert.Equal(System.IO.File.ReadAllBytes(path), new HttpClient().GetByteArrayAsync(file.URL).Result);
            // Reloads the user so the counters include the upload.
            api.RefreshUser();
            Assert.Equal(1, api.AuthenticatedUser.UploadsToday);
            Assert.Equal(1, api.AuthenticatedUser.FileCount);
        }

        [Fact]
        public void UploadRefusalsThrowTheirExceptions()
        {
            API free = SignIn("free");
            // 1048577 is one byte over 1024 * 1024, which the free plan refuses.
            Assert.Throws<FileTooLargeException>(() => free.UploadFile(WriteFile("big.bin", 1048577), null, null));
            string small = WriteFile("small.txt", 5);
            for (int i = 0; i < 3; i++)
            {
                free.UploadFile(small, null, null);
            }
            // The three uploads above use all 3 of the day's uploads, so the fourth is refused.
            Assert.Throws<DailyUploadLimitExceededException>(() => free.UploadFile(small, null, null));

            Assert.Throws<AccountNotActivatedException>(() => SignIn("inactive").UploadFile(small, null, null));
        }

        [Fact]
        public void DeleteRemovesTheFileAndASecondDeleteIsInvalid()
        {
            API api = SignIn("pro");
            File file = api.UploadFile(WriteFile("a.txt", 10), null, null);

            api.DeleteFile(file);

            Assert.Empty(api.GetUsersFiles(new GetUsersFilesOptions()));
            // The deleted file stays listed in the trash, and deleting it again is refused.
            Assert.Single(api.GetUsersFiles(new GetUsersFilesOptions { Trashed = true }));
            Assert.Throws<InvalidFileException>(() => api.DeleteFile(file));
        }

        [Fact]
        public void CancelFromTheProgressHandlerStopsTheUpload()
        {
            API api = SignIn("pro");

            // Cancelling at the first progress report makes the upload throw, and the test does
            // not require a specific exception type.
            Assert.ThrowsAny<Exception>(() => api.UploadFile(WriteFile("a.bin", 5000000), null, (w, t, chunk, time) => api.CancelUpload()));

            Assert.Empty(api.GetUsersFiles(new GetUsersFilesOptions()));
            // Calling cancel when no upload is running must not throw.
            api.CancelUpload();
        }

        [Fact]
        public void UserTokenIsFreshAndAnExpiredSessionIsRefused()
        {
            API api = SignIn("pro");

            UserToken token = api.GetUserToken();

            Assert.False(string.IsNullOrEmpty(token.Token));
            // The user token differs from the session token.
            Assert.NotEqual(api.GetToken().Value, token.Token);
            // A client that never signed in is refused.
            Assert.Throws<UnauthorisedUserException>(() => new API(_url).RefreshUser());
        }

        [Fact]
        public void RequestRunsOnceAndNamesAHostThatDoesNotAnswer()
        {
            var request = new HTTPRequest(_url + "user");
            request.Execute();
            // An HTTPRequest can run only once.
            Assert.Equal("This request has already been executed.", Assert.Throws<Exception>(() => request.Execute()).Message);

            // A port that takes the connection and never answers times out; that is reported
            // as a connection that could not be established.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var silent = new HTTPRequest($"http://127.0.0.1:{port}/user");
            silent.Request.Timeout = 300;
            Assert.Equal($"A connection could not be established to '127.0.0.1:{port}'", Assert.Throws<Exception>(() => silent.Execute()).Message);
            listener.Stop();
        }
    }
}

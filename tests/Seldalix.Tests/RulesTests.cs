/*
 * Unit tests for client-side rules that need no server: query-string building, error JSON parsing,
 * User's size formatting and remaining uploads, and File's equality and thumbnail choice.
 */
using System;
using System.Collections.Generic;
using Seldalix;
using Xunit;

namespace Seldalix.Tests
{
    public class RulesTests
    {
        [Fact]
        public void QueryStringLeavesOutNullsAndWritesBoolsLowerAndDatesInUtc()
        {
            // The UTC time is converted to local time so the test checks that ToQueryString writes
            // it back as UTC with a Z suffix on any machine.
            var before = new DateTime(2026, 3, 1, 14, 30, 0, DateTimeKind.Utc).ToLocalTime();

            // Trashed is set to false, not left null, so it is written, while unset options are
            // left out.
            string query = Helpers.ToQueryString(new GetUsersFilesOptions { PerPage = 5, All = true, Trashed = false, Before = before });

            // Colons in the date are percent-encoded as lowercase %3a.
            Assert.Equal("perpage=5&all=true&trashed=false&before=2026-03-01T14%3a30%3a00Z", query);
            // With every option null the result is an empty string.
            Assert.Equal("", Helpers.ToQueryString(new GetUsersFilesOptions()));
        }

        [Fact]
        public void ErrorJsonIsReadOrFallsBackTo500()
        {
            Error error = Helpers.ParseErrorJSON("{\"error\": {\"message\": \"Too big\", \"code\": 413}}");
            Assert.Equal(413, error.Code);
            Assert.Equal("Too big", error.Message);

            // Text that is not JSON, or JSON without an "error" member, falls back to code 500.
            Assert.Equal(500, Helpers.ParseErrorJSON("<html>Bad gateway</html>").Code);
            Assert.Equal(500, Helpers.ParseErrorJSON("{\"message\": \"no error member\"}").Code);
        }

        [Fact]
        public void UserFormatsTheSizeLimitAndCountsUploadsLeft()
        {
            Assert.Equal("512b", new User { MaxFileSize = 512 }.FormattedMaxFileSize);
            // 2097152 is 2 * 1024 * 1024, so sizes are formatted in binary units.
            Assert.Equal("2Mb", new User { MaxFileSize = 2097152 }.FormattedMaxFileSize);

            // With no daily allowance the result is 1, whatever UploadsToday is.
            Assert.Equal(1, new User { DailyUploadAllowance = null, UploadsToday = 50 }.UploadsRemaining);
            Assert.Equal(2, new User { DailyUploadAllowance = 3, UploadsToday = 1 }.UploadsRemaining);
            // 3 minus 5 is held at 0 instead of going negative.
            Assert.Equal(0, new User { DailyUploadAllowance = 3, UploadsToday = 5 }.UploadsRemaining);
        }

        [Fact]
        public void FilesAreEqualByIdAndPickTheirThumbnail()
        {
            var file = new File { ID = "a1", Name = "photo.jpg" };
            // Files with the same ID are equal even when their names differ.
            Assert.Equal(file, new File { ID = "a1", Name = "other.txt" });
            Assert.NotEqual(file, new File { ID = "b2", Name = "photo.jpg" });
            // Without Thumbs, the thumbnail URL ends with the extension taken from the file name.
            Assert.EndsWith("?extension=.jpg", file.Thumbnail);

            file.Thumbs = new Dictionary<string, string> { { "150x", "https://thumbs.example/a1.jpg" } };
            // A "150x" entry in Thumbs is used as the thumbnail directly.
            Assert.Equal("https://thumbs.example/a1.jpg", file.Thumbnail);
        }
    }
}

/*
 * Checks that TestConnection returns true with the owner's real password and false with a wrong
 * one, which shows that a failed login is reported as false rather than thrown.
 */
namespace PostgisArchiveManager.Tests
{
    using Xunit;

    [Collection("PostGIS")]
    public class LoginTests : IClassFixture<PostGisDatabase<LoginTests>>
    {
        private readonly PostGisDatabase _db;

        public LoginTests(PostGisDatabase<LoginTests> db)
        {
            _db = db;
        }

        [Fact]
        public void TestConnectionIsTrueOnlyWithTheRightPassword()
        {
            Assert.True(new DbPostGIS(PostGisDatabase.Host, PostGisDatabase.Port, _db.Name, _db.Owner, PostGisDatabase.OwnerPassword).TestConnection());
            Assert.False(new DbPostGIS(PostGisDatabase.Host, PostGisDatabase.Port, _db.Name, _db.Owner, "wrong").TestConnection());
        }
    }
}

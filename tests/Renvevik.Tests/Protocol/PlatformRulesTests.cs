/*
 * Checks the platform protocol's shared rules on sample values: account names and passwords,
 * character names and delete confirmation, realm types and the shape of a join ticket. Each Check
 * method returns a list of problems that is empty when the value passes.
 */
using Renvevik.Protocol.Platform;

namespace Renvevik.Tests.Protocol;

public class PlatformRulesTests
{
    [Fact]
    public void AccountNamesAndPasswords()
    {
        Assert.Empty(AccountRules.CheckUsername("Ash_42"));
        Assert.NotEmpty(AccountRules.CheckUsername("ab"));
        Assert.NotEmpty(AccountRules.CheckUsername("9lives"));
        Assert.NotEmpty(AccountRules.CheckUsername("SuperAdmin"));
        Assert.Empty(AccountRules.CheckPassword("a long phrase", "Ash_42"));
        Assert.NotEmpty(AccountRules.CheckPassword("short", "Ash_42"));
        Assert.NotEmpty(AccountRules.CheckPassword("my Ash_42 pass", "Ash_42"));
    }

    [Fact]
    public void CharacterNames()
    {
        // Surrounding spaces are accepted, and a name equal to an entry in the given list fails
        // regardless of case.
        Assert.Empty(CharacterRules.CheckName(" Adli ", ["Boar"]));
        Assert.NotEmpty(CharacterRules.CheckName("Ad li", []));
        Assert.NotEmpty(CharacterRules.CheckName("boar", ["Boar"]));
        Assert.NotEmpty(CharacterRules.CheckName("Oathday", []));
        // Delete confirmation ignores case but needs the whole name.
        Assert.True(CharacterRules.ConfirmsDelete("ADLI", "Adli"));
        Assert.False(CharacterRules.ConfirmsDelete("Adl", "Adli"));
    }

    [Fact]
    public void RealmTypesAndJoinTicketShape()
    {
        Assert.True(RealmRules.IsValidType("pve"));
        Assert.False(RealmRules.IsValidType("PvE"));
        // A ticket must be exactly JoinTickets.Length characters long; '-' and '_' are allowed,
        // '=' is not.
        Assert.True(JoinTickets.IsWellFormed(new string('a', JoinTickets.Length - 2) + "-_"));
        Assert.False(JoinTickets.IsWellFormed(new string('a', JoinTickets.Length - 1) + "="));
        Assert.False(JoinTickets.IsWellFormed(new string('a', JoinTickets.Length + 1)));
    }
}

/*
 * Checks signing in once a day, mail attachments that can be taken only once, and speeding up an
 * adventure. Each result is read back through Login's money and gem. Mails are sent from the
 * service side on its loop, not through the socket.
 */
using BelnoLor;
using Newtonsoft.Json.Linq;
using Xunit;
using static Xunit.Assert;
using E = EasyGame.ServiceException;

namespace Tests;

public class MailTests
{
    Client c = new();
    JToken G(string m, params object[] a) => c.Call("IGameService." + m, a);

    [Fact]
    public void SignOnce()
    {
        Equal(1, (int)G("Sign")["days"]);
        True((bool)G("GetSignInfo")["signed"]);
        Throws<E>(() => G("Sign"));
        Equal(1100, (int)G("Login")["money"]);
    }

    [Fact]
    public void MailPaidOnce()
    {
        // ContinueWith turns SendMail's task into one that yields 0 whatever its outcome, so
        // Server.Run gets a typed result and a failure in SendMail is not rethrown here.
        Server.Run(() => Server.Cmd.SendMail(1, c.Key.pid, "1:5").ContinueWith(t => 0));
        // The last argument shows up in the mail detail that is checked after the first mail is
        // deleted.
        Server.Run(() => ((IBelnoLorService)Server.Service).SendMail(c.Key, MailType.公会通过, "", "1:7", "G"));
        int id = (int)G("GetMails")[0]["id"];
        G("GetMailAttachments", id);
        // The attachment of the same mail cannot be taken twice.
        Throws<E>(() => G("GetMailAttachments", id));
        G("GetMailsAttachments");
        Equal(1012, (int)G("Login")["money"]);
        G("DeleteMail", id);
        Equal("你已加入帮派 G", (string)G("GetMails")[0]["detail"]);
    }

    [Fact]
    public void AdventureSpeedup()
    {
        G("BeginAdventure", 1);
        // Finishing without speedup right after the start is refused. Finishing with speedup works
        // once.
        Throws<E>(() => G("FinishAdventure", false));
        G("FinishAdventure", true);
        Throws<E>(() => G("FinishAdventure", true));
        Equal(470, (int)G("Login")["gem"]);
        Equal(1300, (int)G("Login")["money"]);
    }
}

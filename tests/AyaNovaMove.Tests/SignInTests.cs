/*
 * Checks V8SignIn's step-by-step sign-in against a test server that asks for a code and a new
 * password. It also checks the local rules for a new password, and how server errors are sorted
 * into a refusal of one record or a failure that ends the pass. Last, it checks that the reasons
 * shown in reports keep the server's status and error code but drop any record contents sent with
 * the request.
 */
using AyaNova.PlugIn.V8;
using Xunit;

namespace AyaNovaMove.Tests
{
    /// <summary>Step 3: signing in to v8 as the SuperUser, and the rules the sign-in rests on.</summary>
    public class SignInTests
    {
        [Fact]
        public void SignInAsksForTheCodeAndANewPasswordWhenTheServerNeedsThem()
        {
            string address;
            // The server asks for the code 123456 and reports itself as hosted.
            var server = Env.Server(out address, "--tfa", "123456", "--hosted");
            try
            {
                var signIn = V8SignIn.Reach(address);
                Assert.True(signIn.DefaultPasswordReported);
                Assert.Equal(V8SignIn.Step.NeedsCode, signIn.SignIn("superuser", "l3tm3in"));
                Assert.Throws<MoveException>(() => signIn.EnterCode("000000"));
                // Spaces inside the code are accepted: "123 456" passes where "000000" was
                // refused.
                Assert.Equal(V8SignIn.Step.NeedsNewPassword, signIn.EnterCode("123 456"));
                // A common password is refused even when both entries match.
                Assert.Contains("common", Assert.Throws<MoveException>(() => signIn.SetNewPassword("Sunshine1!", "Sunshine1!")).Message);
                Assert.Equal(V8SignIn.Step.SignedIn, signIn.SetNewPassword(Env.Password, Env.Password));
                Assert.Equal(TargetKind.Hosted, signIn.Finish());
                // After Finish, MoveToV8.ServerDbId holds this server's id, the value that file
                // queues are stamped with.
                Assert.Equal(server.ServerDbId, MoveToV8.ServerDbId);

                // A second reach shows the change held: the starting password is no longer
                // reported or accepted, the new one is, and the code is still asked for.
                var again = V8SignIn.Reach(address);
                Assert.False(again.DefaultPasswordReported);
                Assert.Contains("didn't accept", Assert.Throws<MoveException>(() => again.SignIn("superuser", "l3tm3in")).Message);
                Assert.Equal(V8SignIn.Step.NeedsCode, again.SignIn("superuser", Env.Password));
                Assert.Equal(V8SignIn.Step.SignedIn, again.EnterCode("123456"));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void NewPasswordRules()
        {
            // Checks against the user superuser and the host acme.hosted.example; a null again
            // means there is no repeated entry to compare.
            string Check(string password, string again = null) => V8SignIn.CheckNewPassword("superuser", password, again, "acme.hosted.example");
            Assert.Null(Check(Env.Password, Env.Password));
            Assert.Contains("at least 8", Check("Ab1!x"));
            Assert.Contains("aren't the same", Check(Env.Password, Env.Password + "x"));
            // The first part of the host name is refused inside a password, and so is the user
            // name.
            Assert.Contains("\"acme\"", Check("Acme-Velvet-2024"));
            Assert.Contains("\"superuser\"", Check("mysuperuser!!"));
            // Runs of one character or of counting digits are refused. So are common words, even
            // with digits and symbols added.
            Assert.Contains("run", Check("12345678"));
            Assert.Contains("run", Check("zzzzzzzz"));
            Assert.Contains("most common", Check("football"));
            Assert.Contains("numbers or symbols added", Check("Football2024!"));
        }

        [Fact]
        public void ServerRefusalsAreOneRecordsProblemButASignOutEndsThePass()
        {
            // A 404 refuses that one record only, while a 401 or a 503 ends the pass.
            Assert.IsType<ApiRejectedException>(ApiErrors.FromResponse("x", System.Net.HttpStatusCode.NotFound, "part/9", "{}"));
            Assert.IsType<ApiFailedException>(ApiErrors.FromResponse("x", System.Net.HttpStatusCode.Unauthorized, "part/9", "{}"));
            Assert.IsType<ApiFailedException>(ApiErrors.FromResponse("x", (System.Net.HttpStatusCode)503, "part/9", "{}"));

            // A sign-out (E2004) reaches the reports as the server's code, and then in plain words;
            // the record's contents that went with the request don't.
            var signedOut = new System.Exception("API call failed after 3 attempts", new ApiFailedException(
                "POST error, code: 401, route: part\r\n{\"error\":{\"code\":\"E2004\"}}\r\nUnauthorized\r\nPOSTED OBJECT:\r\n{\"name\":\"Secret widget E1234\"}"));
            // SafeReason takes the 401 and E2004 from the inner exception's message and nothing
            // else from it.
            Assert.Equal("AyaNova 8 refused access (HTTP 401, E2004).", V8.SafeReason(signedOut));
            Assert.Equal(MoveReport.SignedOut, MoveReport.Reason(signedOut));
            // A stop has its own wording, and a plain exception's message isn't passed through.
            Assert.Equal("stopped by the user.", V8.SafeReason(new MoveStoppedException("Stopped")));
            Assert.DoesNotContain("secret", V8.SafeReason(new System.Exception("Secret widget")), System.StringComparison.OrdinalIgnoreCase);
        }
    }
}

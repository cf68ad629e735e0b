using Multiplayer;
using Multiplayer.Account;
using Multiplayer.Data;

namespace Server
{
   /// <summary>
   /// One determination of who may join a session, decided once per join and carried through the rest of the admission, so that everything
   /// downstream of that check agrees on it rather than deciding again at its own time.
   /// </summary>
   internal sealed class JoinDecision
   {
      /// <summary>
      /// Kind decides which other fields are set. Ignore and Dispatcher carry nothing else.
      /// </summary>
      public JoinDecisionKind Kind;

      /// <summary>The data of the play to be run – the train, the route.</summary>
      public OperatorData Operator;

      /// <summary>The account recognised for the operator; zero where there was none.</summary>
      public int AccountId;

      /// <summary>The display name the account is bound to.</summary>
      public string UserName;

      /// <summary>
      /// These three are set only by RejectVersion, where RequiredVersion is never null.
      /// </summary>
      public string RequiredVersion;
      public bool PredatesLogin;
      public bool HoldForOldGame;

      public static JoinDecision Ignore() => new JoinDecision { Kind = JoinDecisionKind.Ignore };
      public static JoinDecision Dispatcher() => new JoinDecision { Kind = JoinDecisionKind.Dispatcher };
      public static JoinDecision AiHost(OperatorData op) => new JoinDecision { Kind = JoinDecisionKind.AiHost, Operator = op };
      /// <summary>
      /// Admit is the only factory that sets AccountId and UserName. Elsewhere they stay 0 and
      /// null.
      /// </summary>
      public static JoinDecision Admit(OperatorData op, int accountId, string userName) => new JoinDecision
      { Kind = JoinDecisionKind.Operator, Operator = op, AccountId = accountId, UserName = userName };

      /// <summary>The game to be run is one this server does not take because of its version.</summary>
      /// <param name="requiredVersion">What it takes; an unset value is stored as empty.</param>
      /// <param name="predatesLogin">Whether the game predates the login message.</param>
      /// <param name="holdForOldGame">Whether the refusal is held for an old game.</param>
      public static JoinDecision RejectVersion(OperatorData op, string requiredVersion, bool predatesLogin, bool holdForOldGame) => new JoinDecision
      { Kind = JoinDecisionKind.VersionRejected, Operator = op, RequiredVersion = requiredVersion ?? string.Empty, PredatesLogin = predatesLogin, HoldForOldGame = holdForOldGame };

      /// <summary>The game to be run is not one this server will run the session with, for the given code, reason and detail.</summary>
      public static JoinDecision Refuse(JoinRefusal code, string reason, string detail) => new JoinDecision
      { Kind = JoinDecisionKind.Refused, Code = code, Reason = reason, Detail = detail };

      /// <summary>
      /// These three are set only by Refuse, which leaves Operator null.
      /// </summary>
      public JoinRefusal Code;
      public string Reason;
      public string Detail;
   }
}

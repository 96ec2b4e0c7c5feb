/*
 * Exception carrying the failing tool's path, its exit code, captured output, the commands it was
 * given and an optional project file path. Both public constructors end in the private one, which
 * stores the output and starts an empty command list before the caller's values are assigned.
 * Message is rebuilt from these fields each time it is read.
 */
using System;
using System.Collections.Generic;

namespace Selbedex.AdvInstExtUtils
{
  [Serializable()]
  public class AiCommandLineException : System.Exception
  {
    private const string FORMATEDMSG = "Invalid process execution \"{0}\" - {1} Arguments/Commands \"{2}\" Return code \"{3}\", Message \"{4}\"";
    private const string COMMANDSSEPARATOR = "#";

    private int mReturnCode;
    private string mMessage;
    private string mAiPath;
    private string mAipFilePath;
    private List<string> mCommands;

    public int ReturnCode { get { return mReturnCode; } }
    public string Output { get { return mMessage; } }

    private const string FORMATEDAIPFILEINFO = "Aip File \"{0}\"";

    public AiCommandLineException(string aAiPath, int aReturnCode, string aOutputMsg, List<string> aCommands, string aAipFilePath = "")
        : this(aOutputMsg)
    {
      mReturnCode = aReturnCode;
      mCommands = aCommands;
      mAiPath = aAiPath;
      mAipFilePath = aAipFilePath;
    }

    /// <summary>
    /// The single-command form wraps the command in a one-element list and delegates to the list
    /// constructor.
    /// </summary>
    public AiCommandLineException(string aAiPath, int aReturnCode, string aOutputMsg, string aCommand, string aAipFilePath = "")
        : this(aAiPath, aReturnCode, aOutputMsg, new List<string>() { aCommand }, aAipFilePath)
    {
    }

    private AiCommandLineException(string aMessage)
    {
      mMessage = aMessage;
      mCommands = new List<string>();
    }

    public override string Message
    {
      get
      {
        // The project-file part is dropped only when the path equals the empty string; a null path
        // passes the check and formats as Aip File "".
        string aAipInfo = mAipFilePath != string.Empty ? string.Format(FORMATEDAIPFILEINFO, mAipFilePath) : string.Empty;
        // Commands are joined with #, so ["a", "b"] shows as a#b, and an empty list gives an empty
        // segment.
        var aCommands = string.Join(COMMANDSSEPARATOR, mCommands);
        return string.Format(FORMATEDMSG, mAiPath, aAipInfo, aCommands, mReturnCode, mMessage);
      }
    }

    /// <summary>
    /// Only the base exception data goes into info; the return code, output, paths and commands are
    /// not written.
    /// </summary>
    public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
    {
      base.GetObjectData(info, context);
    }
  }
}

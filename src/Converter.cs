using System;
using System.Reflection;


namespace ImlxCioConverter
{
    /// <summary>
    /// Reports the outcome of a conversion call, so each static wrapper in Converter returns a
    /// Result instead of letting an exception reach the caller.
    /// </summary>
    public class Result
    {
        public bool IsOK;
        public String Message;
        public Result(bool _ok, String _message)
        {
            IsOK = _ok;
            Message = _message;
        }
        public Result()
        {
            IsOK = true;
            Message = null;
        }
        /// <summary>
        /// Failure carries the exception text and its stack trace joined by a newline, giving the
        /// caller diagnostic detail without the exception object.
        /// </summary>
        public Result(Exception e)
        {
            IsOK = false;
            Message = e.Message + Environment.NewLine + e.StackTrace;
        }
    }

    public class Converter
    {
        public Converter()
        {
        }

        /// <summary>
        /// Each wrapper below calls one converter inside a try block and turns any exception into a
        /// failed Result, so callers must check IsOK before using the out values.
        /// </summary>
        public static Result ConvertToOnline(string offlineFormatXML, out string onlineFormatXML,
                                            bool anime, out String animation, bool debug = false)
        {
            // The animation text is set before the try, so this out parameter already has a value
            // if the catch path returns.
            animation = String.Empty;
            try{
                onlineFormatXML = OfflineToOnline.convert(offlineFormatXML, anime, out animation, debug);
            }
            catch(Exception e){
                // The out parameter must be set on every return path, so a failed conversion hands
                // back null rather than partial output.
                onlineFormatXML = null;
                return new Result(e);
            }
            return new Result();
        }

        /// <summary>
        /// Animation is an input here, the counterpart of the string that ConvertToOnline hands
        /// out.
        /// </summary>
        public static Result ConvertToOffline(string onlineFormatXML, out string offlineFoematXML,
                                              bool anime, String animation, bool debug = false)
        {
            try{
                offlineFoematXML = OnlineToOffline.convert(onlineFormatXML, anime, animation, debug);
            }
            catch(Exception e){
                offlineFoematXML = null;
                return new Result(e);
            }
            return new Result();
        }

        /// <summary>
        /// Same pattern for mblock-to-MathML conversion: null output and a failed Result on any
        /// exception.
        /// </summary>
        public static Result ConvertToMathml(String mblockString, out String mathmlString)
        {
            try{
                mathmlString = MblockToMathml.convert(mblockString);
            }
            catch(Exception e){
                mathmlString = null;
                return new Result(e);
            }
            return new Result();
        }

        public static Result ConvertToMblock(String mathmlString, out String mblockString)
        {
            try{
                mblockString = MathmlToMblock.convert(mathmlString);
            }
            catch(Exception e){
                mblockString = null;
                return new Result(e);
            }
            return new Result();
        }

        public static Result SplitUserDic(String offlineString, out String newOfflineString,
                                          out String userdic, bool debug = false)
        {
            // Both out strings come from splitUserDic on success; on failure both are set to null.
            try{
                OfflineToOnline.splitUserDic(offlineString, out newOfflineString, out userdic, debug);
            }
            catch(Exception e){
                newOfflineString = null;
                userdic = null;
                return new Result(e);
            }
            return new Result();
        }

        public static Result IntegrateUserDic(String onlineString, String userDic, out String newOnlineString,
                                              bool debug = false)
        {
            try{
                // Integrates the user dictionary string into the online string, the reverse of
                // SplitUserDic.
                OnlineToOffline.integrateUserdic(onlineString, userDic, out newOnlineString, debug);
            }
            catch(Exception e){
                newOnlineString = null;
                return new Result(e);
            }
            return new Result();
        }

        /// <summary>
        /// Reads the version from the executing assembly's metadata and returns it in dotted string
        /// form.
        /// </summary>
        public static String Version()
        {
            var assm = System.Reflection.Assembly.GetExecutingAssembly();
            AssemblyName asmName = assm.GetName();
            Version version = asmName.Version;
            return version.ToString();
        }
    }
}

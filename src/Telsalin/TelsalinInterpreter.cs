using Telsalin.CoreBridge;

namespace Telsalin
{
    public class TelsalinInterpreter : Interpreter
    {
        /// <summary>
        /// Create a TelsalinInterpreter which loads additional dotnet assemblies from the path.
        /// </summary>
        /// <param name="path"></param>
        public TelsalinInterpreter(string path) : base(path, null)
        {
        }
        /// <summary>
        /// Create a TelsalinInterpreter.
        /// </summary>
        public TelsalinInterpreter() : base(null, null)
        {
        }
    }
}

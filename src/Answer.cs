using System.Collections.Generic;

namespace CommunicationInterfaces
{
    /// <summary>
    /// Answer of the reader as read by readAnswer: one string per line, with CRC and line end removed
    /// </summary>
    public class Answer
    {
        public List<string> answerstrings = new List<string>();
    }
}

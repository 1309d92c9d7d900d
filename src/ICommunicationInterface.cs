namespace CommunicationInterfaces
{
    /// <summary>
    /// Communication interface to be implemented by every class that wants to be an interface from reader to computer
    /// </summary>
    public interface ICommunicationInterface
    {
        /// <summary>
        /// Sets the baud rate of the communication interface
        /// Throws an exception if the baud rate is invalid or couldn't be set
        /// </summary>
        void setBaudRate(int baudRate);
        /// <summary>
        /// Sends the string specified in parameter value formatted with 
        /// - a space at the end
        /// - a CRC computed across all bytes
        /// - a newline string at the end.
        /// Will throw an exception if the string passed is null or if there was an error writing to the port.
        /// </summary>
        void sendRequest(string _outputBuffer);
        /// <summary>
        /// Reads an answer from the reader that is split up at 0x0d (\r)
        /// Checks for correct CRC and for error messages inside the answer.
        /// Throws an exception if CRC is incorrect
        /// </summary>
        /// <returns>An instance of the class Answer that contains the answer split up at 0x0d</returns>
        Answer readAnswer();
        /// <summary>
        /// Sends a specified number of bytes from an array to the port
        /// Will throw an exception if the write operation failed
        /// </summary>
        /// <param name="DataBytes">An array containing the data to be sent</param>
        /// <param name="offset">Offset from which to start counting in the array</param>
        /// <param name="count">Number of bytes to send</param>
        void send(byte[] DataBytes, int offset, int count);
        /// <summary>
        /// Sends a string to the port
        /// Will throw an exception if the write operation failed
        /// </summary>
        void send(string _outputBuffer);
        /// <summary>
        /// Reads a specified number of bytes 
        /// Will throw an exception if the read operation failed
        /// </summary>
        byte[] read(int count);
        /// <summary>
        /// Reads everything from the port until empty or the specified newline string is found
        /// </summary>
        string read();
        /// <summary>
        /// Sets the string that is used for newlines when reading
        /// </summary>
        /// <param name="newlinestring"></param>
        void setnewline(string newlinestring);
        /// <summary>
        /// Closes the connection
        /// </summary>
        void CloseConnection();

    }
}

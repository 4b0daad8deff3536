/*
 * Exception types for motor board errors; MotorHomingException, which the homing sequence raises,
 * derives from MotorBoardException, so catching the latter catches both.
 */
using System;

namespace Mint.Hardware
{
    internal class MotorHomingException : MotorBoardException
    {
        public MotorHomingException(string message) : base(message)
        {
        }

        public MotorHomingException()
        {
        }
    }

    internal class MotorBoardException : Exception
    {
        public MotorBoardException(string message) : base(message)
        {
        }

        public MotorBoardException()
        {
        }
    }
}

/*
 * An Exception subclass whose only member is a constructor that passes a message to the base
 * class.
 */
namespace Google.GData.Tasks {
    using System;
    
    
    public class AuthTokenException : Exception {
        
        public AuthTokenException(string message) : 
                base(message) {
        }
    }
}

using System;

namespace JalveVel.Edge {
  /// <summary>
  /// Carries no extra data; the constructors pass straight through to Exception.
  /// </summary>
  [Serializable]
  class UserCodeException : Exception {
    public UserCodeException() : base() {
    }

    public UserCodeException(string message) : base(message) {
    }

    public UserCodeException(string message, Exception innerException) : base(message, innerException) {
    }
  } // end of class UserCodeException
} // end of namespace Edge

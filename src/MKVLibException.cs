using System;

namespace MKVLibrary {
  /// <summary>
  /// Raised by MKVLib for a file it cannot handle, or a debug file it cannot open.
  /// </summary>
  public class MKVLibException : Exception {
    public MKVLibException(string message) : base(message) {
    }// End of MKVLibException constructor
  }// End of MKVLibException
}// End of MKVLibrary namespace

namespace System.Runtime.CompilerServices {
  using System;

  /// <summary>
  /// Indicates that the attributed method is an extension method.
  /// </summary>
  /// http://msdn.microsoft.com/en-us/library/bb384041.aspx

  [ AttributeUsage(
        AttributeTargets.Assembly
      | AttributeTargets.Class
      | AttributeTargets.Method
    ) ]
    internal sealed class ExtensionAttribute : Attribute {}
}

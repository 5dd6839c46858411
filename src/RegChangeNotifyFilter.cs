/*
 * Bit flags naming kinds of registry change, combinable with bitwise OR.
 */
using System;
using System.Security.Cryptography;
using Microsoft.Win32;
using RestSharp;
using Microsoft.Win32.SafeHandles;

[Flags]
public enum RegChangeNotifyFilter
{
    Key = 1,
    Attribute = 2,
    Value = 4,
    Security = 8
}

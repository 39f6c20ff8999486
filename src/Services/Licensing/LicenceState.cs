/*
 * Defines the six states that a licence value can take.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace GarmeTo.POS.Services.Licensing;

public enum LicenceState { NotEnrolled, Unlicensed, Valid, Grace, Expired, Tampered }

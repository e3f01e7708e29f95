/*
 * Holds the update feed address and a pinned RSA public key in the XML modulus-and-exponent form
 * that StartupUpdate.VerifyManifest accepts in the self-test.
 */
namespace SecretCapture {
 internal static class UpdateChannel {
  /// <summary>
  /// HTTPS, since the self-test shows StartupUpdate.Https rejecting plain HTTP addresses.
  /// </summary>
  internal static readonly string FeedUrl="https://updates.example/update.xml";
  internal static readonly string PublicKey="<RSAKeyValue><Modulus>1L6GBMDpF2/RFdkV++YEDzKxHc4ec1lFgSYlkmvxqg20cgvdScOJd8Ty6QLew1UThRmM252NfBRA3NvXLM0tJnNKEFTGIJs+qTE6BqfUVjWoSWTd1qp8IKw2DkClP+BaOD33kNNaPeFqh1NYXENOxqjrns1g6vkKMyB1bI8sL47WrJ1pOquxMfd9PcWZ7vP/k83faaHxQwhBu+dA222P3xqt8rh7Q7Fzl+8qW0XF5TqeLEUwJyT/L+1TcAzL6bcC3RU6yVZKCoMfxhFeHU8+n7iJ6jlHTLCwr2hXd5DTDPp3ws7kVICm6nNeLzwrC1D686oCIb6wOkzcAPQjZ38phSg4Ledm9iUfpfPGGNUv4hK14HxChg4LAmniOOLUxBaE8SJMtxDHT3UiEXpilJszOgbUck9oTbcFcYZQyzkinmp/3j9hE4i5DWx4gZfj+iffyidiwCti6AdJ7U3P5N91I7X3B31WeQxYu0Teij18awBUz+OVu6LCZ6ecxs/11okd</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
 }
}

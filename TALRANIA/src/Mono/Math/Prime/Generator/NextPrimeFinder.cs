/*
 * Starts the sequential prime search from a copy of the BigInteger passed as context, with its low
 * bit set so it is odd; a null context throws.
 */
namespace Mono.Math.Prime.Generator {
    using System;

    internal class NextPrimeFinder : SequentialSearchPrimeGeneratorBase {
        // Methods
        protected override BigInteger GenerateSearchBase(int bits, object Context) {
            if (Context == null) {
                throw new ArgumentNullException("Context");
            }
            BigInteger a = new BigInteger((BigInteger) Context);
            a.setBit(0);
            return a;
        }
    }
}

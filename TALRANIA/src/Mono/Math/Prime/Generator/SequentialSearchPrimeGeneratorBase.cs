/*
 * Finds a probable prime by taking an odd search base and stepping it up by 2 until a candidate
 * passes each filter in turn. The base is a random number of the requested bit size unless a
 * subclass overrides GenerateSearchBase. The filters are: a cheap residue check against the primes
 * 3 to 29, trial division by smallPrimes up to TrialDivisionBounds, the IsPrimeAcceptable hook,
 * and finally PrimalityTest at the current Confidence. The loop only exits by returning a
 * candidate.
 */
namespace Mono.Math.Prime.Generator {
    using System;

    internal class SequentialSearchPrimeGeneratorBase : PrimeGeneratorBase {
        // Methods
        protected virtual BigInteger GenerateSearchBase(int bits, object Context) {
            BigInteger bi = BigInteger.genRandom(bits);
            bi.setBit(0);
            return bi;
        }

        /// <summary>
        /// Generates a new prime numeral of the requested bit length.
        /// </summary>
        /// <param name="bits">The bit length of the prime numeral.</param>
        /// <returns>The prime number.</returns>
        public override BigInteger GenerateNewPrime(int bits) {
            return this.GenerateNewPrime(bits, null);
        }

        public virtual BigInteger GenerateNewPrime(int bits, object Context) {
            BigInteger searchBase = this.GenerateSearchBase(bits, Context);
            // 3234846615 equals 3·5·7·11·13·17·19·23·29, so c carries the base's remainder modulo
            // all nine primes at once, and each test on the small uint c matches the same test on
            // the big number.
            uint c = searchBase % 3234846615;
            int trialDivisionBounds = this.TrialDivisionBounds;
            uint[] smallPrimes = BigInteger.smallPrimes;
            PrimalityTest primalityTest = this.PrimalityTest;
            while (true) {
                if (((((c % 3) != 0) && ((c % 5) != 0)) && (((c % 7) != 0) && ((c % 11) != 0))) && ((((c % 13) != 0) && ((c % 17) != 0)) && (((c % 19) != 0) && ((c % 23) != 0))) && ((c % 29) != 0)) {
                    bool divisible = false;
                    // Stops at the first table entry above TrialDivisionBounds (4000 by default),
                    // so larger primes are left to the probabilistic test.
                    for (int i = 9; i < smallPrimes.Length; i++) {
                        if (smallPrimes[i] > trialDivisionBounds) {
                            break;
                        }
                        if ((searchBase % smallPrimes[i]) == 0) {
                            divisible = true;
                            break;
                        }
                    }
                    // The subclass hook runs before the primality test, so cheap rejections skip
                    // the costlier test.
                    if (!divisible && this.IsPrimeAcceptable(searchBase, Context)) {
                        ConfidenceFactor confidence = this.Confidence;
                        if (primalityTest(searchBase, confidence)) {
                            return searchBase;
                        }
                    }
                }
                // Keeps c equal to the new base's residue without a BigInteger division; e.g. c =
                // 3234846614 becomes 3234846616, wraps to 1. c never exceeds the modulus, so
                // adding 2 cannot overflow a uint.
                c += (uint) 2;
                if (c >= 3234846615) {
                    c -= 3234846615;
                }
                searchBase.Incr2();
            }
        }

        protected virtual bool IsPrimeAcceptable(BigInteger bi, object Context) {
            return true;
        }
    }
}

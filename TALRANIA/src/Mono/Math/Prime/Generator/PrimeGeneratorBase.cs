namespace Mono.Math.Prime.Generator {
    using System;

    /// <summary>
    /// This class is the base class of a prime number generator. It ensures the prime number passes a sequence of primality tests.
    /// </summary>
    internal abstract class PrimeGeneratorBase {
        // Properties
        /// <summary>
        /// Gets the confidence factor associated with the primality test(s) used in the generator.
        /// </summary>
        /// <returns>A value of the ConfidenceFactor enumeration representing the confidence factor.</returns>
        public virtual ConfidenceFactor Confidence {
            get {
                return ConfidenceFactor.Medium;
            }
        }

        /// <returns>A primality test.</returns>
        /// <summary>Gets an instance of a primality test to perform on the candidate prime.</summary>
        public virtual PrimalityTest PrimalityTest {
            get {
                return new PrimalityTest(PrimalityTests.SmallPrimeSppTest);
            }
        }

        /// <summary>
        /// Gets the bounds for trial division.
        /// </summary>
        public virtual int TrialDivisionBounds {
            // Default bound for the trial-division scan; primes above it are left to the primality
            // test.
            get {
                return 4000;
            }
        }

        // Methods
        /// <summary>
        /// Generates a new prime numeral of the requested bit length.
        /// </summary>
        /// <param name="bits">The bit length of the prime numeral.</param>
        /// <returns>The prime number.</returns>
        public abstract BigInteger GenerateNewPrime(int bits);
        /// <summary>
        /// Subjects a candidate prime to post trial division tests.
        /// </summary>
        /// <param name="bi">The numeral to test for primality.</param>
        /// <returns>true if the numeral is probably prime; otherwise false.</returns>
        protected bool PostTrialDivisionTests(BigInteger bi) {
            // Reads both properties on each call, so an override of either changes which test runs
            // and how strict it is.
            PrimalityTest primalityTest = this.PrimalityTest;
            ConfidenceFactor confidence = this.Confidence;
            return primalityTest(bi, confidence);
        }
    }
}

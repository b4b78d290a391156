/*
 * Wraps one shared System.Random, created on first use of the class, behind a private constructor
 * so that every caller draws from the same sequence through Instance; each Next overload forwards
 * its bounds to Random unchanged.
 */
using System;

namespace JalveVel.Core
{
    internal class RandomGenerator
    {
        private Random random;
        private RandomGenerator()
        {
            random = new Random();
        }

        private static readonly RandomGenerator singleton = new RandomGenerator();

        public static RandomGenerator Instance
        {
            get
            {
                return singleton;
            }
        }

        public int Next()
        {
            return random.Next();
        }

        public int Next(int maxValue)
        {
            return random.Next(maxValue);
        }

        public int Next(int minValue, int maxValue)
        {
            return random.Next(minValue, maxValue);
        }
    }
}

using PeterO.Cbor;

namespace AlveTor
{
    // CBOR for WebAuthn attestation objects and COSE keys, handed on to PeterO.Cbor.
    internal static class Cbor
    {
        // A map of the pairs in the order given.
        public static object Map(params object[] keysAndValues)
        {
            CBORObject m = CBORObject.NewOrderedMap();
            for (int i = 0; i < keysAndValues.Length; i += 2)
                m.Add(CBORObject.FromObject(keysAndValues[i]), CBORObject.FromObject(keysAndValues[i + 1]));
            return m;
        }

        public static byte[] Encode(object o)
        {
            return ((CBORObject)o).EncodeToBytes();
        }
    }
}

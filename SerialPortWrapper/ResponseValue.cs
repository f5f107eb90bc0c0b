/*
 * An immutable key/value pair with value equality. Two instances are equal when their keys and
 * their values are each equal by object.Equals, which also treats two nulls as equal. ToString
 * prints "key: value".
 */
using System;

namespace SerialPortWrapper {
    public readonly struct ResponseValue : IEquatable<ResponseValue> {
        public readonly object Key;
        public readonly object Value;

        public ResponseValue(object key, object value) {
            Key = key;
            Value = value;
        }

        public bool Equals(ResponseValue other) {
            return Equals(Key, other.Key) && Equals(this.Value, other.Value);
        }

        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj)) return false;
            // Null and boxed values of any other type are never equal to a ResponseValue.
            return obj is ResponseValue && Equals((ResponseValue)obj);
        }

        public override int GetHashCode() {
            unchecked {
                // Null parts hash as 0. The key hash is multiplied by 397 before the XOR, so
                // swapping key and value usually changes the hash.
                return ((Key != null ? Key.GetHashCode() : 0) * 397) ^
                       (Value != null ? Value.GetHashCode() : 0);
            }
        }

        public static bool operator ==(ResponseValue left, ResponseValue right) {
            return left.Equals(right);
        }

        public static bool operator !=(ResponseValue left, ResponseValue right) {
            return !left.Equals(right);
        }

        public override string ToString() {
            return Key + ": " + Value;
        }
    }
}

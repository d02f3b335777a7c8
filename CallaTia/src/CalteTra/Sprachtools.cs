/*
 * Routes string translation through three static delegates that callers may assign at any time.
 * Each method returns the key unchanged when its delegate is unset or throws, so a lookup failure
 * reaches the caller as the plain key.
 */
using System;

namespace CalteTra {
	public delegate String TranslateDelegate(String key);
	public delegate String TranslateParamDelegate(String key, params Object[] variablen);
	public delegate String TranslateVarDelegate(String key);
	public class Sprachtools {
		public static TranslateDelegate       translateDelegate;
		public static TranslateVarDelegate    translateVarDelegate;
		public static TranslateParamDelegate translateParamDelegate;

		public static String Translate(String key) {
			try {
				return (translateDelegate == null) ? key : translateDelegate(key);
			} catch {
				return key;
			}
		}
		public static String Translate(String key, params Object[] variablen) {
			try {
				// Without a delegate the key is used as a format string, so Translate("{0} Stück",
				// 3) gives "3 Stück". A pattern such as "{1}" with one argument makes
				// String.Format throw, and the raw key comes back.
				return (translateParamDelegate == null) ? String.Format(key, variablen) : translateParamDelegate(key, variablen);
			} catch {
				return key;
			}
		}
		public static String TranslateVar(String key) {
			try {
				return (translateVarDelegate == null) ? key : translateVarDelegate(key);
			} catch {
				return key;
			}
		}
	}
}

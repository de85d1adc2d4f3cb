/*
 * Declares a public class with no members and no behavior of its own.
 */
using MJGameFramework.Core;
using UnityEngine;

public class MMKVWrapperToIOS
{

}

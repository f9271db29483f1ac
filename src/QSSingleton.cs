/*
 * Base for singletons where the subclass T passes itself as the type argument: CreateInstance
 * builds the one instance, Instance returns it or null, and DestroyInstance calls its OnDestroy
 * hook then clears it.
 */
#region

using System;

#endregion

public class QSSingleton<T> where T : QSSingleton<T>, new()
{
    protected static T instance;

    protected QSSingleton()
    {
        if (instance != null)
            throw new InvalidOperationException("Cannot create duplicated singleton object!");
    }

    public static T Instance
    {
        get { return instance; }
    }

    public static void CreateInstance()
    {
        if (instance == null)
            instance = new T();
    }

    public static void DestroyInstance()
    {
        if (instance == null)
            return;

        instance.OnDestroy();

        instance = null;
    }

    public virtual void OnDestroy()
    {
    }
}

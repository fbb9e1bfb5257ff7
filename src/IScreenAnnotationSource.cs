/*
 * Exposes a read-only annotation list and an event raised when it changes.
 */
using System;
using System.Collections.Generic;

namespace IxvoLin;

public interface IScreenAnnotationSource
{
    IReadOnlyList<ScreenAnnotation> ScreenAnnotations { get; }

    event Action ScreenAnnotationsChanged;
}

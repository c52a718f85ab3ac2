/*
 * Builds storyboards that slide an element horizontally by animating the X offset of its
 * TranslateTransform from one value to another over 200 milliseconds with an exponential ease-out.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace Evnelor.Translator.WPF
{
    public class AnimationFactory
    {
        /// <summary>
        /// Each access creates a new factory, so callers share no state.
        /// </summary>
        public static AnimationFactory Instance
        {
            get
            {
                return new AnimationFactory();
            }
        }

        /// <summary>
        /// The parameter order puts the destination before the start value. The target must already
        /// have a TranslateTransform as its RenderTransform, or the property path cannot resolve
        /// when the storyboard begins.
        /// </summary>
        public Storyboard GetAnimation(DependencyObject target, double to, double from)
        {
            var storyboard = new Storyboard();

            Storyboard.SetTargetProperty(storyboard, new PropertyPath("(TextBlock.RenderTransform).(TranslateTransform.X)", new Object[] { }));
            Storyboard.SetTarget(storyboard, target);

            var doubleAnimation = new DoubleAnimationUsingKeyFrames();

            EasingDoubleKeyFrame fromKeyFrame = new EasingDoubleKeyFrame(from);
            fromKeyFrame.EasingFunction = new ExponentialEase() {
                    EasingMode = EasingMode.EaseOut
            };
            fromKeyFrame.KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(0));


            EasingDoubleKeyFrame toKeyFrame = new EasingDoubleKeyFrame(to);
            toKeyFrame.EasingFunction = new ExponentialEase()
            {
                EasingMode = EasingMode.EaseOut
            };
            toKeyFrame.KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200));

            doubleAnimation.KeyFrames.Add(fromKeyFrame);
            doubleAnimation.KeyFrames.Add(toKeyFrame);
            
            storyboard.Children.Add(doubleAnimation);

            return storyboard;
        }
    }
}

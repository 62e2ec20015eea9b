/*
 * Finds the signed-in account picture in a mail web page and checks where it sits. LocateScript
 * runs in the page and returns either null or an object whose fields match AvatarRectangle;
 * IsSafeRectangle re-applies the same size and placement limits on the C# side.
 */
using System.Linq;
namespace ZenviTix.WebShell;

/// <summary>
/// Coordinates are viewport pixels from getBoundingClientRect; Source holds the image URL, the SVG
/// href or the CSS background value.
/// </summary>
public sealed record AvatarRectangle(double X,double Y,double Width,double Height,double ViewportWidth,double ViewportHeight,string Source);

/// <summary>
/// The script returns null on any origin outside its fixed list. Otherwise it walks each account
/// control and its descendants and returns the first element that has a loaded image at least 16
/// natural pixels wide, an SVG href or a url() background. That element must be visible and not
/// transparent and pass the size and top-right limits. It must also be the element hit at its own
/// centre, or sit inside the button hit there.
/// </summary>
public static class ProviderAvatar
{
    // The DOM walker owns the visual definition. C# captures only the geometry.
    public const string LocateScript = """
(() => {
  const gmail=location.origin==='https://mail.google.com';
  const yahoo=location.origin==='https://mail.yahoo.com';
  if(!gmail&&!yahoo&&!['https://outlook.cloud.microsoft','https://outlook.office.com','https://outlook.office365.com','https://outlook.live.com'].includes(location.origin))return null;
  const roots=yahoo?'#ybarAccountMenuOpener,[data-test-id=profile-button]':gmail?'a[aria-label^="Google Account:"],button[aria-label^="Google Account:"]':'#owa-me-control-container,#O365_MainLink_Me,#O365_MainLink_MePhoto,#mectrl_main_trigger,#mectrl_headerPicture,#mectrl_headerPictureImage,[data-testid="person-picker"],[data-automationid="AccountManager"],[data-automation-id="AccountManager"],button[aria-label*="account" i],[role="button"][aria-label*="account" i],button[aria-label*="profile" i],button[title*="account" i],[role="banner"] img[src*="GetPersonaPhoto" i],[role="banner"] img[src*="userphoto" i],header img[src*="GetPersonaPhoto" i]';
  // Microsoft also renders its photo as a CSS background on the account
  // control itself. Search only account controls in the top-right chrome.
  const candidates=new Set();
  for(const root of document.querySelectorAll(roots)){
    for(const child of root.querySelectorAll('img,image,span,div'))candidates.add(child);
    candidates.add(root);
  }
  for(const img of candidates) {
    const isImage=img.tagName==='IMG'; const isSvg=img.tagName.toLowerCase()==='image';
    if(isImage&&(!img.complete||img.naturalWidth<16))continue;
    const style=getComputedStyle(img);
    const source=isImage?img.currentSrc:isSvg?(img.getAttribute('href')||img.getAttribute('xlink:href')):style.backgroundImage;
    if(!source||(!isImage&&!isSvg&&!/^url\(/.test(source))||style.visibility!=='visible'||Number(style.opacity)===0)continue;
    const r=img.getBoundingClientRect();
    if(r.width<20||r.height<20||r.width>192||r.height>192||r.top<0||r.bottom>160||r.left<innerWidth*.6||Math.abs(r.width-r.height)>8||r.right>innerWidth)continue;
    const hit=document.elementFromPoint(r.left+r.width/2,r.top+r.height/2);
    if(hit!==img&&!img.contains(hit)&&!hit?.closest('button,[role="button"],#O365_MainLink_Me,#mectrl_main_trigger')?.contains(img))continue;
    return {X:r.left,Y:r.top,Width:r.width,Height:r.height,ViewportWidth:innerWidth,ViewportHeight:innerHeight,Source:source};
  }
  return null;
})()
""";
    /// <summary>
    /// Also rejects non-finite values and viewports under 400 by 160. In a viewport 1000 pixels
    /// wide, X must be at least 600, and a 40 by 47 rectangle fails because its sides differ by
    /// more than 8.
    /// </summary>
    public static bool IsSafeRectangle(AvatarRectangle r) =>
        new[]{r.X,r.Y,r.Width,r.Height,r.ViewportWidth,r.ViewportHeight}.All(double.IsFinite)
        && r.ViewportWidth >= 400 && r.ViewportHeight >= 160
        && r.Width >= 20 && r.Height >= 20 && r.Width <= 192 && r.Height <= 192
        && Math.Abs(r.Width - r.Height) <= 8
        && r.X >= r.ViewportWidth * 0.6 && r.Y >= 0 && r.Y + r.Height <= 160 && r.X + r.Width <= r.ViewportWidth;
}
